using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using System.Windows.Forms;
using SelveNor.Localization;
using SelveNor.Settings;
using SelveNor.WinUI;
using SelveNor.Wcf;
using SelveNor.Services.UiServices;
using Microsoft.Win32;

namespace SelveNor
{
	public partial class frmViewOperations : NotificationForm
	{
		private readonly ViewOperations innerControl;
		private readonly CliInstanceManager cliManager = new CliInstanceManager();

		public frmViewOperations()
		{
			InitializeComponent();
			FormUtils.FixDpi(this);

			this.innerControl = new ViewOperations();
			this.innerControl.Dock = DockStyle.Fill;
			this.Controls.Add(this.innerControl);

			// Taking the inner control's size before FirstInit lets FirstInit record it as the
			// size to restore on first show.
			this.Size = this.innerControl.Size;
			this.Icon = this.notifyIcon.Icon;

			// Called here as well as from OnHandleCreated. The firstInit flag makes it run only
			// once, whichever comes first.
			this.FirstInit();

			Utils.ExecuteAndLogError(this.ApplyResources);

			// A missing policy value counts as false, so the tray icon stays visible.
			var autoHideIcon = SettingsHelper.GetBoolPolicySetting(MigrationUtils.Instance.CurrentSettings, "HideAgentSysTrayIcon") ?? false;
			if (autoHideIcon)
			{
				this.notifyIcon.Visible = false;
			}

			// The tray icon goes with the window. Mono's NotifyIcon does not join the window's container, so
			// nothing disposed it and its finalizer (X calls) could hang the end of the process.
			this.Disposed += ( sender, e ) => this.notifyIcon.Dispose();

			var notificationHelper = new NotifyIconUI( this.notifyIcon, this, this.timerNotify );
			notificationHelper.AutoHideIcon = autoHideIcon;

			// Make sure these UiHelpers intended for a default, local Send UI use only notifications private to the SelveNor Agent instance, and don't attempt to trigger the Send UI.
			ClassFactory.Instance.Reregister<IUiHelper>( notificationHelper );
			( (UiHelperWinFormBase) MigrationUtils.Instance.UiHelper ).NotificationHelper = notificationHelper;

			// Handle culture changes made by other processes.
			MigrationUtils.Instance.CultureChanged += this.SharedSettings_CultureChanged;
		}

		public void InitializeHandle()
		{
			if (!this.IsHandleCreated)
				this.CreateHandle();
		}

		protected override void OnHandleCreated( EventArgs e )
		{
			base.OnHandleCreated( e );
		}
		
		private void SharedSettings_CultureChanged( object sender, EventArgs e )
		{
			FormUtils.ExecuteOnUiThread( this, this.ApplyResources );
		}

		private void ApplyResources()
		{
			using (var localization = this.Localize())
			{
				var localizer = localization.ControlLocalization;

				this.Text = localization.AssemblyLocalization.GetString("AppCaption");
				localizer.ApplyResources(this, "$this");
				string ASText = Text;
				this.notifyIcon.Text = ASText;
				this.contextMenuStrip.Text = ASText;
				this.notifyIcon.Icon = this.Icon;

				localizer.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
				localizer.ApplyResources(this.tsShow, "tsShow");
				localizer.ApplyResources(this.tsConfigure, "tsConfigure");
				localizer.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
				localizer.ApplyResources(this.tsExit, "tsExit");
				localizer.ApplyResources(this.notifyIcon, "notifyIcon");

				localizer.ApplyResources(this.btnClose, "btnClose");

				var uiCommandVisibilityWorker = new JaldeTroUiCommandVisibilityWorker(MigrationUtils.Instance.CurrentSettings);
				// The configuration is the Options command.
				var enabled = uiCommandVisibilityWorker.GetVisibility(JaldeTroUiCommand.Options);
				if (enabled != null)
					tsConfigure.Visible = enabled.Value;
			}

			this.innerControl.ApplyResources();
		}

		protected override void OnFormClosed( FormClosedEventArgs e )
		{
			base.OnFormClosed( e );
			
			MigrationUtils.Instance.CultureChanged -= this.SharedSettings_CultureChanged;

			// The base OnFormClosing cancels every close except Windows shutdown, Task Manager and
			// Application.Exit. So reaching here means the whole application is ending.
			Application.Exit();
		}

		private void tsShow_Click( object sender, EventArgs e )
		{
			this.ShowOrConfigure();
		}

		private void ShowOrConfigure()
		{
			var currentSettings = MigrationUtils.Instance.SettingsProvider.CurrentSettings;
			// Without an API key there is nothing to show, so the login is offered instead.
			if (String.IsNullOrEmpty(currentSettings.ResolvedApiKey))
			{
				this.DoConfigure();
			}
			else
			{
				// Attempt up to 3 times in case doing Application.DoEvents() is needed to complete the Show.
				for (int i = 0; i < 3; i++)
				{
					this.Show();
					Application.DoEvents();
					if (this.Visible)
						break;
				}
			}
		}

		private void DoConfigure()
		{
			MigrationUtils.Instance.UiHelper.ShowLogin(this, MigrationUtils.Instance.SettingsProvider, ShowLoginBehavior.Default, DisplayConfigRequest.Async);
		}

		private void tsConfigure_Click( object sender, EventArgs e )
		{
			this.DoConfigure();
		}

		private void tsExit_Click( object sender, EventArgs e )
		{
			Application.Exit();
		}

		private void notifyIcon1_MouseDoubleClick( object sender, MouseEventArgs e )
		{
			ShowOrConfigure();
		}

		private void frmViewQueue_DragOver( object sender, DragEventArgs e )
		{
			GetDroppedFiles( e );
		}

		private void frmViewQueue_DragEnter( object sender, DragEventArgs e )
		{
			GetDroppedFiles( e );
		}

		private void frmViewQueue_DragDrop( object sender, DragEventArgs e )
		{
			var files = GetDroppedFiles(e);
			if (files == null)
				return;

			switch (files.Length)
			{
				case 0:
					return;
				// A single existing file is uploaded straight away with the current session. A
				// single directory, or an error while checking, falls through to the drop dialog.
				case 1:
					try
					{
						if (File.Exists(files[0]))
						{
							UploadAttachments(files, this.innerControl.CreateSessionInfo());
							return;
						}
					}
					catch { }

					break;
			}

			var sessionInfo = this.innerControl.CreateSessionInfo();
			// ZipFiles is nullable and is only ever raised to true here, never reset to false.
			if (sessionInfo.ZipFiles != true) // Might be true if; 0) Already true.
			{
				try // 1) Any of the dropped items are already a directory.
				{
					foreach (string file in files)
					{
						if (Directory.Exists(file))
						{
							sessionInfo.ZipFiles = true;
							break;
						}
					}
				}
				catch
				{
				}
			}
			
			// Create may return null, in which case the drop is silently ignored.
			var dropForm = frmConfigureDrop.Create( files, sessionInfo );
			if ( dropForm != null )
			{
				FormUtils.SetBottomRightLocation( dropForm );
				dropForm.Show( this );
			}
		}

		/// <summary>
		/// Directories contribute only their top-level files; subfolders are not descended. Paths
		/// that are neither a file nor a directory are dropped, so the result may be empty.
		/// </summary>
		private static FileSourceInfo[] ConvertFiles(string[] files)
		{
			List<FileSourceInfo> copies = new List<FileSourceInfo>();
			foreach (string file in files)
			{
				if (Directory.Exists(file))
				{
					foreach (string f in Directory.GetFiles(file))
						copies.Add(new FileSourceInfo(f));
				}
				else if (File.Exists(file))
				{
					copies.Add(new FileSourceInfo(file));
				}
			}
			return copies.ToArray();
		}


		public static void UploadAttachments(string[] files, SessionInfo sessionInfo)
		{
			Program.UploaderService.UploadAttachments(sessionInfo, ConvertFiles(files), null);
		}

		private static string[] GetDroppedFiles( DragEventArgs e )
		{
			string[] files = e.Data.GetData( DataFormats.FileDrop ) as string[];
			if ( files != null && files.Length > 0 )
			{
				// Masking with AllowedEffect yields None when the drag source does not permit
				// copying.
				e.Effect = DragDropEffects.Copy & e.AllowedEffect;
				return files;
			}
			e.Effect = DragDropEffects.None;
			return null;
		}

		private void button1_Click( object sender, EventArgs e )
		{
			Close();
		}

		private void timerCLI_Tick( object sender, EventArgs e )
		{
			this.RunCli();
		}

		private void RunCli()
		{
			// Skipping while busy keeps timer ticks (every 100 s) from starting overlapping runs.
			if (!this.backgroundWorkerCLILaunch.IsBusy)
				this.backgroundWorkerCLILaunch.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on a worker thread, so it must not touch form controls.
		/// </summary>
		private void backgroundWorkerCLILaunch_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			SharedSettings settings = MigrationUtils.Instance.CurrentSettings;
			var data = new CliShareSyncData
			{
				Settings = settings,
				FilePath = settings.SyncTarget,
				ShareID = settings.SyncShare,
				SyncMode = settings.SyncMode
			};

			cliManager.EnsureCliRunning(data);

			AutoShutDownManager.DispatchCloseAgent(settings);
		}

		private void tsConfigureSync_Click(object sender, EventArgs e)
		{
			var currentSettings = MigrationUtils.Instance.SettingsProvider.CurrentSettings;
			if (string.IsNullOrEmpty(currentSettings.ResolvedApiKey))
			{
				this.DoConfigure();
			}
			else
			{
				using (var dlg = new frmConfigureSync())
				{
					var result = dlg.ShowDialog(this);
					if (result == DialogResult.OK)
					{
						this.RunCli();
					}
				}
			}
		}

		private void frmViewOperations_FormClosed(object sender, FormClosedEventArgs e)
		{
		}

		static class AutoShutDownManager
		{
			private const string AutoCloseAgentPolicy = "CloseAgentOnQuitOutlook";

			private static bool DetectOutlookProcessRunning()
			{
				using (var p = OutlookHelper.GetOutlookProcess())
				{
					return p != null;
				}
			}

			public static void DispatchCloseAgent(SharedSettings settings)
			{
				// Only a policy that reads as true enables auto-close. An integer value of 2
				// switches to checking for the Outlook process. Any other value, or an exception
				// in that check, falls back to the idle timeout below.
				if (SettingsHelper.GetBoolPolicySetting(settings.Settings, AutoCloseAgentPolicy) == true)
				{
					bool toClose = false;

					var uploaderService = Program.UploaderService;
					bool useDefault = true;
					Utils.ExecuteAndLogError(() =>
						{
							var intValue = SettingsHelper.GetIntPolicySetting(settings.Settings, AutoCloseAgentPolicy);
							if (intValue == 2)
							{
								toClose = !DetectOutlookProcessRunning();
								if (toClose)
								{
									Utils.TraceInformation("Need to close Agent due to CloseAgentOnQuitOutlook=2 as Outlook process is not running");
								}
								useDefault = false;
							}
						}
					);
					if (useDefault)
					{
						var lastOp = uploaderService?.LastOperation;
						if (lastOp != null)
						{
							// The default is 300 s. For example, a last operation at 10:00:00 with
							// 300 s closes the agent only after 10:05:00. The sum is converted to
							// UTC before being compared with UtcNow.
							int timeoutSec = SettingsHelper.GetIntPolicySetting(settings.Settings, AutoCloseAgentPolicy + "TimeoutSec") ?? 300;
							var closeDtUtc = (lastOp.Value).Add(TimeSpan.FromSeconds(timeoutSec)).ToUniversalTime();
							toClose = (closeDtUtc < DateTime.UtcNow);
							if (toClose)
							{
								// When Outlook is closed, there are no more Agent operations/activity, so LastOperation can
								// be used to determined whether a configurable amount of time has elapsed since the last operation.

								// However, Outlook can also be closed when an email is in the middle of being sent, in which
								// case this approach is unsafe.

								Utils.TraceInformation($"Need to close Agent due to {AutoCloseAgentPolicy} as more than {timeoutSec:0} seconds have elapsed since last operation at {lastOp.Value:s}. Change policy value to 2 to make it check for Outlook process running.");
							}
						}
						else // Need to establish LastOperation Date/Time
						{
							// Calling Ping to establish LastOperation even though we're pretty sure user has closed Outlook.
							// This is in case the Agent isn't busy doing uploads.

							// The first Ping, is essential for establishing LastOperation Date/Time so normal time elapsed caculations can occur.

							uploaderService.Ping();
						}
					}
					if (toClose)
					{
						Utils.TraceInformation("Closing Agent due to CloseAgentOnQuitOutlook");

						uploaderService.TerminateAgent();
					}
				}
			}
		}
	}
}
