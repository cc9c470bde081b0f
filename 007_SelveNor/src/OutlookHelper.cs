using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor
{
	class OutlookHelper : IDisposable
	{
		Application application;

		const string RegistryPath = @"Software\SelveNor";
		const string OutlookLaunchPathRegistryValueName = "OutlookLaunchPath";

		/// <summary>
		/// Only an OUTLOOK process in this user's session counts. Instances in other sessions are
		/// ignored, and null is returned when none match.
		/// </summary>
		public static Process GetOutlookProcess()
		{
			var processes = Process.GetProcessesByName("OUTLOOK");

			int currentSessionId;
			using (var myProcess = Process.GetCurrentProcess())
			{
				currentSessionId = myProcess.SessionId;
			}
			return processes.FirstOrDefault(p => p.SessionId == currentSessionId);
		}

		public void Dispose()
		{
			ReleaseApplication();
		}

		void ReleaseApplication()
		{
			WindowsUtilities.SafeReleaseComObject(application);
			application = null;
		}

		/// <summary>
		/// Starts a second instance of the running executable. Returns null when Outlook is not
		/// running in this session.
		/// </summary>
		public static Process StartOutlookShellProcess()
		{
			var proc = GetOutlookProcess();
			if (proc == null)
				return null;

			// http://stackoverflow.com/questions/7648864
			return Process.Start(proc.MainModule.FileName);
		}

		public bool OutlookStartedViaCom { get; private set; }

		static string GetPathFromRegistry()
		{
			using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, false))
			{
				return rk?.GetValue(OutlookLaunchPathRegistryValueName) as string;
			}
		}

		static void SetPathInRegistry(string outlookLaunchPath)
		{
			var baseKey = Microsoft.Win32.Registry.CurrentUser;
			using (var rk = baseKey.OpenSubKey(RegistryPath, true) ?? baseKey.CreateSubKey(RegistryPath))
			{
				rk.SetValue(OutlookLaunchPathRegistryValueName, outlookLaunchPath);
			}
		}

		/// <summary>
		/// Returns true once Outlook has an active window reachable through COM, and false if the
		/// process exits first. There is no other timeout.
		/// </summary>
		bool LaunchAndValidateOutlook(string shellExPath)
		{
			Process started;
			try
			{
				started = Process.Start(shellExPath);
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return false;
			}
			using (var proc = started)
			{
				// Polling starts only after the new process has become input-idle.
				proc.WaitForInputIdle();
				// Wait until the Outlook Com Object can be retrieved

				while (!proc.HasExited)
				{
					if (application == null)
						GetOutlookApplicationAsActiveObject();

					if (application != null)
					{
						var window = application.ActiveWindow();
						if (window != null)
						{
							WindowsUtilities.SafeReleaseComObject(window);
							return true;
						}
					}
					else
					{
						// Pumps messages while waiting so this thread's UI keeps responding.
						System.Windows.Forms.Application.DoEvents();
					}

					// Without Refresh, HasExited would not pick up a later exit.
					proc.Refresh();
				}
			}
			return false;
		}

		/// <summary>
		/// The order is: attach to a running instance, then try the stored path, then start via COM
		/// to learn the real executable path. That instance is quit, Outlook is relaunched
		/// normally, and the path is stored.
		/// </summary>
		public void EnsureOutlookRunning()
		{
			if (application == null)
				GetApplicationObject(false);

			if (application == null)
			{
				var path = GetPathFromRegistry();
				if (!string.IsNullOrEmpty(path) && LaunchAndValidateOutlook(path))
				{
					// OK outlook is running, and .exe exists, and opened within time, we're OK.
					return;
				}

				// If we now don't have an application object, then something has gone wrong, let's try to start it automatically.
				if (application == null)
					StartApplicationAsCom();

				// Quit the application we started
				using (var proc = GetOutlookProcess())
				{
					path = proc.MainModule.FileName;
					application.Quit();
					ReleaseApplication();

					// Wait for the application to really go away
					proc.WaitForExit();
				}

				// Now launch regular Outlook, and check 
				if (LaunchAndValidateOutlook(path))
				{
					// This path is the real OutlooK.exe path of the running outlook process
					SetPathInRegistry(path);
				}
			}
		}

		void GetOutlookApplicationAsActiveObject()
		{
			try
			{
				// When no instance is registered, this throws COMException and application stays
				// null.
				application = Marshal.GetActiveObject("Outlook.Application") as Application;
			}
			catch (COMException)
			{
			}
		}

		public void GetApplicationObject(bool allowStartCom)
		{
			// An active object is looked for only when Outlook runs in this session.
			if (GetOutlookProcess() != null)
				GetOutlookApplicationAsActiveObject();

			if (allowStartCom && application == null)
			{
				StartApplicationAsCom();
			}
		}

		void StartApplicationAsCom()
		{
			// Another initialization option, works even if Outlook isn't installed (to some extent) and doesn't induce
			// the Outlook application security dialog (since Outlook isn't started via com)
			// During test, local outlook computer, using XP, worked fine, server 2003 - no, had to launch 
			// outlook proper. If we are to go down this road, we must by all means avoid initializing down in tags -
			// wait for a time when we need a com object.
			application = (Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
			OutlookStartedViaCom = true;
		}
	}
}
